/*
 * One cute pet catalog entry with shape id, names, category, description, flags, optional actions
 * JSON and SHA-256 strings for assets. StandSha256 starts empty, while WalkSha256 may be null.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CutePetCatalogEntryDto
{
    public JsonElement? Actions { get; set; }
    public string? WalkSha256 { get; set; }
    public string StandSha256 { get; set; } = "";
    public bool IsDragonGirl { get; set; }
    public string Category { get; set; } = "";
    public string? Name { get; set; }
    public int ShapeId { get; set; }
    public string? Description { get; set; }
    public string EditorName { get; set; } = "";
    public bool IsSpecialPet { get; set; }
}
