/*
 * One player visible on a map, with position, flight, move speed and appearance data.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlayerDto
{
    public long PlayerId { get; set; }
    public string? Name { get; set; }
    public string? Title { get; set; }
    public string Model { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public bool Flying { get; set; }
    /// <summary>
    /// Defaults to 1, which is neutral, so a value of 1.5 would mean half again as fast.
    /// </summary>
    public float MoveSpeedMultiplier { get; set; } = 1f;
    public ModelEntityViewDto? ModelView { get; set; }
    public string? OfficialWardrobeJson { get; set; }
    /// <summary>
    /// Maps a slot number to raw JSON, kept as JsonElement so each slot can have its own shape.
    /// </summary>
    public Dictionary<int, JsonElement>? EquipmentSlots { get; set; }
    public int? ClassicRideShapeId { get; set; }
    public int? ClassicRideOrnamentId { get; set; }
    public string? ClassicRideDyeJson { get; set; }
    public bool HasXiangruiEquipped { get; set; }
}
